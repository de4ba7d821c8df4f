/*
 * Blueprint list request with an optional category filter.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2ListBlueprintsRequestDto
{
    public string? CategoryFilter { get; set; }
}
