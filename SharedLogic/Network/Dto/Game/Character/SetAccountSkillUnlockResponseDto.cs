/*
 * Unlock outcome: success, unlocked life skill and cultivation name lists that start empty, an
 * optional reason, and optional LifeForge and cultivation sync data.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetAccountSkillUnlockResponseDto
{
    public bool Success { get; set; }
    public List<string> UnlockedLifeSkills { get; set; } = new();
    public List<string> UnlockedCultivations { get; set; } = new();
    public string? Reason { get; set; }
    public LifeForgeDto? LifeForge { get; set; }
    public CultivationSyncDto? CultivationSync { get; set; }
}
