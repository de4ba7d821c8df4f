/*
 * Carries only the bag index for a deposit-all.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemDepositAllRequestDto
{
    public int BagIndex { get; set; }
}
