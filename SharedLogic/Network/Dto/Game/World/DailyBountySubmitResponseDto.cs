/*
 * Submit reply with Ok and ErrorCode, a bonus item id and name, and an optional bounty snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountySubmitResponseDto
{
    public bool Ok { get; set; }
    public int ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int BonusItemId { get; set; }
    public string? BonusItemName { get; set; }
    public DailyBountySyncDto? Sync { get; set; }
}
