/*
 * Accept reply using Ok and an int ErrorCode rather than Success, plus an optional snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountyAcceptResponseDto
{
    public bool Ok { get; set; }
    public int ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public DailyBountySyncDto? Sync { get; set; }
}
