/*
 * Asks to raise a pet by a number of levels, naming a character and a target account.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LevelUpPetRequestDto
{
    public long CharacterId { get; set; }
    public int Levels { get; set; }
    public long TargetAccountId { get; set; }
}
