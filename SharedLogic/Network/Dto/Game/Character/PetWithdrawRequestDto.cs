/*
 * Asks to move a pet out of the storage page at PageIndex to a character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetWithdrawRequestDto
{
    public long CharacterId { get; set; }
    public long PetId { get; set; }
    public int PageIndex { get; set; }
}
