/*
 * Asks to raise a character by a number of levels, with a NoExpCost flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LevelUpRequestDto
{
    public long CharacterId { get; set; }
    public int Levels { get; set; }
    public bool NoExpCost { get; set; }
}
