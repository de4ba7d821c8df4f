/*
 * Asks to grant a character of a model string at a level to an account.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantCharacterRequestDto
{
    public string Model { get; set; } = "";
    public int Level { get; set; }
    public long TargetAccountId { get; set; }
}
