/*
 * Progress change Delta for a character, with a target account id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAdvanceProgressRequestDto
{
    public long CharacterId { get; set; }
    public int Delta { get; set; }
    public long TargetAccountId { get; set; }
}
