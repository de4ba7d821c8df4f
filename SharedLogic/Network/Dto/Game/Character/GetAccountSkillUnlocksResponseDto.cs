/*
 * Returns unlocked life skills and cultivations as string lists that start empty, with Success or
 * Reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetAccountSkillUnlocksResponseDto
{
    public bool Success { get; set; }
    public List<string> UnlockedLifeSkills { get; set; } = new();
    public List<string> UnlockedCultivations { get; set; } = new();
    public string? Reason { get; set; }
}
