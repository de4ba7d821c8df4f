/*
 * Returns a character's skill skin catalog, or a failure reason. It holds the available sets, each
 * listing its skills, plus the learned skill ids, the icon per skill and references to UI assets.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetSkillSkinCatalogResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public List<SkillSkinSetDto> Sets { get; set; } = new();
    /// <summary>Set id worn per rule skill id.</summary>
    public Dictionary<string, string>? Equipped { get; set; }
    /// <summary>
    /// Plain skill ids, so a caller can check which skills the character has learned.
    /// </summary>
    public List<string>? LearnedSkillIds { get; set; }
    /// <summary>Icon id per rule skill id.</summary>
    public Dictionary<string, int>? SkillIcons { get; set; }
    public Dictionary<string, OfficialAssetRefDto>? UiAssets { get; set; }
}

public class SkillSkinSetDto
{
    public string SetId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? IconSha256 { get; set; }
    public List<SkillSkinSkillDto> Skills { get; set; } = new();
}
