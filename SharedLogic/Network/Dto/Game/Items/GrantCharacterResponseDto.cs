/*
 * Grant result: success, an optional reason and an optional character snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantCharacterResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CharacterDto? Character { get; set; }
}
