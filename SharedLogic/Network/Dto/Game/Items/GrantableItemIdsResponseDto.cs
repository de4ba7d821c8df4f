/*
 * A success flag and the item id list; Ids starts empty, not null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantableItemIdsResponseDto
{
    public bool Success { get; set; }
    public List<int> Ids { get; set; } = new();
}
