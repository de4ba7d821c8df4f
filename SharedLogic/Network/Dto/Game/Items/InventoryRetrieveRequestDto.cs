/*
 * Names one overflow entry by its long OverflowId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class InventoryRetrieveRequestDto
{
    public long OverflowId { get; set; }
}
