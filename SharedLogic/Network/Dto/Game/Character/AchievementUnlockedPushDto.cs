/*
 * Notice of one unlocked achievement or milestone, with display text, toast tier, stars and
 * points. IsPreview flags preview entries, and this type is also used for
 * AchievementDebugResponseDto.PreviewUnlocks.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementUnlockedPushDto
{
    public string? AchievementId { get; set; }
    public int ReincarnationSeq { get; set; }
    public string? CategoryId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? FlavorDesc { get; set; }
    public string? ToastTier { get; set; }
    public bool IsMilestone { get; set; }
    public bool IsPreview { get; set; }
    public int StarDifficulty { get; set; }
    public int Points { get; set; }
}
