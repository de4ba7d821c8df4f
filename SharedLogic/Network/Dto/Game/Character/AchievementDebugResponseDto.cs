/*
 * Debug result with Ok, a Message or ErrorMessage, an optional Sync, and PreviewUnlocks given as
 * AchievementUnlockedPushDto entries.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementDebugResponseDto
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public AchievementSyncDto? Sync { get; set; }
    public List<AchievementUnlockedPushDto>? PreviewUnlocks { get; set; }
}
