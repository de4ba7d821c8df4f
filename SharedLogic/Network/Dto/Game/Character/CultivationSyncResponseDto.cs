/*
 * Success flag plus the cultivation Sync, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CultivationSyncResponseDto
{
    public bool Success { get; set; }
    public CultivationSyncDto? Sync { get; set; }
}
