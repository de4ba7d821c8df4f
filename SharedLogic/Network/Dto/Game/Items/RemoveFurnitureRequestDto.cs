/*
 * Furniture removal request naming one entry by its Index.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RemoveFurnitureRequestDto
{
    public int Index { get; set; }
}
