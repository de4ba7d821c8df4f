/*
 * Snapshot of a bounty window: window key, character level, refresh minutes and item list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>每日悬赏快照。</summary>
public class DailyBountySyncDto
{
    public string? WindowKey { get; set; }
    public int CharacterLevel { get; set; }
    public float RefreshMinutes { get; set; }
    public List<DailyBountyItemDto>? Items { get; set; }
}
