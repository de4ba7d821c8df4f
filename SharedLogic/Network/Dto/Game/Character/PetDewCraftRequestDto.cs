/*
 * Dew craft request: a count and an optional client operation id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetDewCraftRequestDto
{
    public int Count { get; set; }
    public string? ClientOpId { get; set; }
}
