/*
 * Reincarnation outcome: success, an optional reason and NewCount.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationExecuteResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int NewCount { get; set; }
}
