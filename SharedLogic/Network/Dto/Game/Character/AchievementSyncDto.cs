/*
 * Snapshot of achievement state: point and count totals, achievement items, category and
 * subcategory tables, milestones, unlocked Xiangrui ids and SteleInscribedName. Milestones stay as
 * raw JsonElement values, so this type does not fix their shape. AchievementCategoryDto below
 * gives each top-level category an id, a name and a sort order.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementSyncDto
{
    public string? SchemaVersion { get; set; }
    public int ReincarnationSeq { get; set; }
    public int TotalPoints { get; set; }
    public int MaxPoints { get; set; }
    public int UnlockedCount { get; set; }
    public int ClaimableCount { get; set; }
    public int TotalCount { get; set; }
    /// <summary>为真时 Items 只是某一分类/子分类的切片。</summary>
    public bool IsFilteredSlice { get; set; }
    public List<AchievementItemDto>? Items { get; set; }
    public List<AchievementCategoryDto>? Categories { get; set; }
    public List<AchievementSubcategoryDto>? Subcategories { get; set; }
    public List<JsonElement>? Milestones { get; set; }
    public List<string>? UnlockedXiangruiIds { get; set; }
    public string? SteleInscribedName { get; set; }
}

public class AchievementCategoryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}
