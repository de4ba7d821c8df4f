/*
 * Post result with a failure reason and the new entry id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PostMessageResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long Id { get; set; }
}
