/*
 * Reply with a success flag and a Follow flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetFollowTeammatesResponseDto
{
    public bool Success { get; set; }
    public bool Follow { get; set; }
}
