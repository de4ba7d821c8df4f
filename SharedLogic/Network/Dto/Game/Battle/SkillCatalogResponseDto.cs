/*
 * Skill catalog reply: either Unchanged for the client's hash, or fresh skills and families as
 * JSON strings with the new hash, the count and the icon tokens.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SkillCatalogResponseDto
{
    public bool Success { get; set; }
    public string? Hash { get; set; }
    public string? SkillsJson { get; set; }
    public string? FamiliesJson { get; set; }
    public Dictionary<string, string>? SkillIconTokens { get; set; }
    public bool Unchanged { get; set; }
    public int Count { get; set; }
    public string? Reason { get; set; }
}
