/*
 * One quest view: its identity, category, status and texts, an optional expiry in Unix seconds,
 * cancel and sort fields, a fuzzy-coordinate hint flag, submit NPC keys, a pending reward choice
 * with its options, and its stages. Every field is nullable except QuestId, SortPriority and the
 * three flags.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestViewDto
{
    public int QuestId { get; set; }
    public string? QuestKey { get; set; }
    public string? Name { get; set; }
    public string? Category { get; set; }
    public string? Status { get; set; }
    public string? Desc { get; set; }
    public string? DetailDescription { get; set; }
    public string? TrackerPrompt { get; set; }
    public long? ExpireUnixSec { get; set; }
    public bool CanCancel { get; set; }
    public string? DecayTierTag { get; set; }
    public string? ReplayCodexEntryId { get; set; }
    public int SortPriority { get; set; }
    public bool HasFuzzyCoordHint { get; set; }
    public List<string>? SubmitNpcKeys { get; set; }
    public bool PendingRewardChoice { get; set; }
    public List<QuestRewardChoiceOptionDto>? RewardChoices { get; set; }
    public List<QuestStageViewDto>? Stages { get; set; }
}
