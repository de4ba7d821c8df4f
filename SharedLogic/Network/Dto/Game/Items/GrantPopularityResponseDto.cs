/*
 * Popularity grant result with success, reason and an optional character snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantPopularityResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CharacterDto? Character { get; set; }
}
