/*
 * An experience amount for a character, plus a target account id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GainExpRequestDto
{
    public long CharacterId { get; set; }
    public long Amount { get; set; }
    public long TargetAccountId { get; set; }
}
