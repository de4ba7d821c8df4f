/*
 * Refresh result with a count and a failure reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RefreshMingleiResponseDto
{
    public bool Success { get; set; }
    public int Count { get; set; }
    public string? Reason { get; set; }
}
