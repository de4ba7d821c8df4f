/*
 * Describes one achievement row: ids, text, difficulty and points, progress as CurrentValue
 * against TargetValue, unlock, claim and hidden flags, and optional reward previews.
 * AchievementRewardPreviewDto, in the same file, gives each reward's resource key, label, amount
 * and item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementItemDto
{
    public string AchievementId { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public string? SubcategoryId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string? FlavorDesc { get; set; }
    public string? ToastTier { get; set; }
    public int StarDifficulty { get; set; }
    public int Points { get; set; }
    /// <summary>
    /// The progress pair is held as long; for example, CurrentValue 3 with TargetValue 10 reads as
    /// 3/10.
    /// </summary>
    public long CurrentValue { get; set; }
    public long TargetValue { get; set; }
    public bool IsUnlocked { get; set; }
    public bool IsClaimed { get; set; }
    public bool IsHidden { get; set; }
    public List<AchievementRewardPreviewDto>? RewardPreviews { get; set; }
}

public class AchievementRewardPreviewDto
{
    public string ResourceKey { get; set; } = "";
    public string Label { get; set; } = "";
    public long Amount { get; set; }
    public int ItemId { get; set; }
}
