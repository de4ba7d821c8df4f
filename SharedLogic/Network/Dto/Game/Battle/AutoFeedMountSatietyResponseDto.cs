/*
 * Reports the feeding result: Success and Reason, the updated mount info, the consumed count, the
 * satiety gained and the count skipped as protected.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoFeedMountSatietyResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
    public int ConsumedCount { get; set; }
    public int SatietyGained { get; set; }
    public int SkippedProtectedCount { get; set; }
}
