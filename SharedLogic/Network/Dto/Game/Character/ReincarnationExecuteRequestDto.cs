/*
 * Asks to perform a reincarnation, carrying only a Confirmed flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationExecuteRequestDto
{
    public bool Confirmed { get; set; }
}
