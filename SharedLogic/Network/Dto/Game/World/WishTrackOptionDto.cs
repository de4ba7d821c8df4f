/*
 * One wish track: its gameplay id and selectable slots, its display texts, run progress as current
 * and maximum rings, weekly used count against the weekly quota, and the locked slot's key and
 * title if a slot is locked.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WishTrackOptionDto
{
    public List<WishSlotOptionDto> Slots { get; set; } = new();
    public string GameplayId { get; set; } = "";
    public string? TrackTitleZh { get; set; }
    public string? NpcLocationZh { get; set; }
    public string? RewardSummaryZh { get; set; }
    public string? DescriptionZh { get; set; }
    public bool IsActiveRun { get; set; }
    public int CurrentRing { get; set; }
    public int MaxRings { get; set; }
    public int WeeklyUsedCount { get; set; }
    public int WeeklyMaxQuota { get; set; }
    public string? LockedSlotKey { get; set; }
    public string? LockedSlotTitleZh { get; set; }
}
