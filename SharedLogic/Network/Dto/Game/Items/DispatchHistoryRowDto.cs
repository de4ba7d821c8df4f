/*
 * One dispatch history row: time, partner name, gameplay title and reward summary texts that
 * default to empty, plus a ring count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DispatchHistoryRowDto
{
    public string TimeTextZh { get; set; } = "";
    public string PartnerNameZh { get; set; } = "";
    public string GameplayTitleZh { get; set; } = "";
    public int RingCount { get; set; }
    public string RewardSummaryZh { get; set; } = "";
}
