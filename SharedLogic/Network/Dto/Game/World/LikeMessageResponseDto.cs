/*
 * Result of a like, giving the caller's current like state and the entry's like count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LikeMessageResponseDto
{
    public bool Success { get; set; }
    public bool Liked { get; set; }
    public int LikeCount { get; set; }
}
