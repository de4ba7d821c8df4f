/*
 * Visibility outcome with optional cute-pet state and character, plus success and reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetCutePetVisibleResponseDto
{
    public bool Success { get; set; }
    public CutePetStateDto? State { get; set; }
    public CharacterDto? Character { get; set; }
    public string? Reason { get; set; }
}
