/*
 * Save outcome: success flag, failure reason and an optional character.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Save;

public class SaveOfficialWardrobeResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CharacterDto? Character { get; set; }
}
