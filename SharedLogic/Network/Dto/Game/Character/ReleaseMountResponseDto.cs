/*
 * Mount release outcome: a success flag and an optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReleaseMountResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
