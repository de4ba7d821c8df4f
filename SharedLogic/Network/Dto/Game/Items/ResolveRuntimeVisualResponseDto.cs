/*
 * Reply to a runtime visual lookup, with Success, Message and ErrorCode and many nullable result
 * sets (item groups and entries, scene effects, aura clips, summon voices, portraits, buff
 * visuals, skill icons, sounds and a status preview), each null unless set; TotalCount is an
 * overall count for paging.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ResolveRuntimeVisualResponseDto
{
    public int TotalCount { get; set; }
    public List<EncyclopediaItemGroupDto>? ItemGroups { get; set; }
    public SceneVisualViewDto? SceneEffects { get; set; }
    public List<AuraClipDto>? AuraClips { get; set; }
    public List<SummonVoiceViewDto>? SummonVoices { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ErrorCode { get; set; }
    public List<EncyclopediaItemViewDto>? ItemEntries { get; set; }
    public Dictionary<string, ModelEntityViewDto>? Portraits { get; set; }
    public Dictionary<string, BuffVisualViewDto>? BuffVisuals { get; set; }
    public Dictionary<string, OfficialAssetRefDto>? SkillIcons { get; set; }
    public Dictionary<string, ResolvedSoundClipDto>? Sounds { get; set; }
    public StatusEncyclopediaPreviewViewDto? StatusEncyclopediaPreview { get; set; }
}

/// <summary>
/// A named group whose Categories list starts empty rather than null.
/// </summary>
public class EncyclopediaItemGroupDto
{
    public string Name { get; set; } = "";
    public List<EncyclopediaItemCategoryDto> Categories { get; set; } = new();
}

/// <summary>
/// One category with id, name and the item ids it lists; the list starts empty.
/// </summary>
public class EncyclopediaItemCategoryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> ItemIds { get; set; } = new();
}

/// <summary>
/// An aura clip keyed by ClipKey, with optional effect id and name.
/// </summary>
public class AuraClipDto
{
    public string ClipKey { get; set; } = "";
    public string? EffectId { get; set; }
    public string? Name { get; set; }
}
