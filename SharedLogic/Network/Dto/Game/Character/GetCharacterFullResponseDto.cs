/*
 * Returns Success or Reason with the CharacterDto snapshot, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetCharacterFullResponseDto
{
    public bool Success { get; set; }
    public CharacterDto? Character { get; set; }
    public string? Reason { get; set; }
}
