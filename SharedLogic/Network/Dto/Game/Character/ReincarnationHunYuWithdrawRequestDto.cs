/*
 * Asks to withdraw from the HunYu slot numbered HunYuSlot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationHunYuWithdrawRequestDto
{
    public int HunYuSlot { get; set; }
}
