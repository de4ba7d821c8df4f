using System.Collections.Generic;

/// <summary>成就分类。</summary>
public record AchievementCategory(
    /// <summary>分类唯一标识。</summary>
    string Id,
    /// <summary>显示名。</summary>
    string Name,
    /// <summary>排序权重。</summary>
    int SortOrder = 0);

/// <summary>成就进度。</summary>
public record AchievementProgress(
    /// <summary>当前累计值。</summary>
    long Current,
    /// <summary>达成目标值。</summary>
    long Target);

/// <summary>成就奖励。</summary>
public record AchievementReward(
    /// <summary>奖励资源标识。</summary>
    string ResourceKey,
    /// <summary>显示名。</summary>
    string Label,
    /// <summary>奖励数量。</summary>
    long Amount);

/// <summary>单条成就（显示模型）。</summary>
public record Achievement(
    /// <summary>成就标识。</summary>
    string Id,
    /// <summary>分类 Id。</summary>
    string CategoryId,
    /// <summary>显示标题。</summary>
    string Title,
    /// <summary>短描述。</summary>
    string ShortDesc,
    /// <summary>星数。</summary>
    int Stars,
    /// <summary>积分。</summary>
    int Points,
    /// <summary>累计进度。</summary>
    AchievementProgress Progress,
    /// <summary>是否已完成。</summary>
    bool Completed,
    /// <summary>完成时间文本。</summary>
    string CompletedTime,
    /// <summary>领取状态。</summary>
    ClaimStatus ClaimStatus,
    /// <summary>隐藏成就。</summary>
    bool IsHidden,
    /// <summary>称号奖励。</summary>
    string TitleReward,
    /// <summary>奖励列表。</summary>
    List<AchievementReward> Rewards);
