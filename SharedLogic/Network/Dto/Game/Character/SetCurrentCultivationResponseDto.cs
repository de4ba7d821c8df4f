/*
 * Outcome: success, an optional reason and optional cultivation sync data.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetCurrentCultivationResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CultivationSyncDto? Sync { get; set; }
}
