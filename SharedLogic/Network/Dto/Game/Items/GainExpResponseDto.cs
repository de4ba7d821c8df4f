/*
 * Experience result: success, an optional character, current and max exp, and whether a level-up
 * is possible.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GainExpResponseDto
{
    public bool Success { get; set; }
    public CharacterDto? Character { get; set; }
    public long CurrentExp { get; set; }
    public long MaxExp { get; set; }
    public bool CanLevelUp { get; set; }
}
