/*
 * Asks for an item description by its integer ItemId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DescribeItemRequestDto
{
    public int ItemId { get; set; }
}
