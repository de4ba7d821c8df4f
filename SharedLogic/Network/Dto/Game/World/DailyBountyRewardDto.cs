/*
 * One item reward: id, count and optional name.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountyRewardDto
{
    public int ItemId { get; set; }
    public int Count { get; set; }
    public string? ItemName { get; set; }
}
