/*
 * AnchorEpochMs is in milliseconds while ShichenSeconds and CycleSeconds are in seconds, so
 * convert units before combining them; the index fields mark the current, day-start and day-end
 * positions.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>day_night_sync：锚点时间 + 周期，客户端按墙钟自算时辰。</summary>
public class DayNightSyncDto
{
    public long AnchorEpochMs { get; set; }
    public int ShichenSeconds { get; set; }
    public int CycleSeconds { get; set; }
    public int ShichenIdx { get; set; }
    public int DayStartIdx { get; set; }
    public int DayEndIdx { get; set; }
    public bool IsNight { get; set; }
}
