/*
 * Describes what a client shows for one model entity. It holds shape ids and action-to-handle maps
 * for the body and for the primary and secondary weapons. It also has avatar and portrait
 * references at several sizes, emote heads, and a cosmetic summary. ModelCosmeticSummaryDto
 * reports which cosmetic kinds exist and carries the option lists for star stages, child outfits
 * and mengying themes. Each option points at an OfficialAssetRefDto icon.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ModelEntityViewDto
{
    public string EntityKey { get; set; } = "";
    public string? EntityToken { get; set; }
    public int ShapeId { get; set; }
    public int? AdvancedShapeId { get; set; }
    public int? VoiceShapeId { get; set; }
    public string? ActorFileId { get; set; }
    public string[]? AvailableActions { get; set; }
    public string[]? NativeAbsentActions { get; set; }
    /// <summary>
    /// The three handle dictionaries start empty rather than null, so lookups need no null check
    /// unless a sender sends null explicitly.
    /// </summary>
    public Dictionary<string, string> ActionHandles { get; set; } = new();
    public Dictionary<string, string> WeaponActionHandles { get; set; } = new();
    public Dictionary<string, string> SecondaryWeaponActionHandles { get; set; } = new();
    public OfficialAssetRefDto? AvatarSmallRef { get; set; }
    public OfficialAssetRefDto? AvatarMediumRef { get; set; }
    public OfficialAssetRefDto? AvatarLargeRef { get; set; }
    public OfficialAssetRefDto? PortraitRef { get; set; }
    public OfficialAssetRefDto? PortraitPpRef { get; set; }
    /// <summary>表情号（字符串）→ 表情头像。</summary>
    public Dictionary<string, OfficialAssetRefDto>? Emotes { get; set; }
    public ModelCosmeticSummaryDto? CosmeticSummary { get; set; }
}

/// <summary>召唤兽外观汇总：星级形象、孩子锦衣、梦影主题。</summary>
public class ModelCosmeticSummaryDto
{
    public bool HasStarStages { get; set; }
    /// <summary>
    /// Nullable, so an unknown child status stays apart from false.
    /// </summary>
    public bool? IsChild { get; set; }
    public bool HasAvatar { get; set; }
    public bool HasOrnamentOrigin { get; set; }
    public bool HasOrnamentJinjie { get; set; }
    /// <summary>种族变种（配色方案）数。</summary>
    public int SchemeCount { get; set; }
    public List<SummonStarStageOptionDto>? StarOptions { get; set; }
    public List<ChildJinyiOptionDto>? ChildJinyiOptions { get; set; }
    public List<MengyingOptionDto>? MengyingOptions { get; set; }
}

public class ChildJinyiOptionDto
{
    public int Shape { get; set; }
    public int SuitId { get; set; }
    public string Name { get; set; } = "";
    public OfficialAssetRefDto? ItemIcon { get; set; }
}

public class MengyingOptionDto
{
    public int ThemeId { get; set; }
    public string Series { get; set; } = "";
    public string Name { get; set; } = "";
    public string VesselName { get; set; } = "";
    public string ShortDesc { get; set; } = "";
    public string StoryDesc { get; set; } = "";
    /// <summary>
    /// The look for this theme; ModelVariantRequestDto picks a theme by MengyingThemeId, not by
    /// shape.
    /// </summary>
    public int ShapeId { get; set; }
    public OfficialAssetRefDto? ItemIcon { get; set; }
}
