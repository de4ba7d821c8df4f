/*
 * Reports Success or a Reason, along with a Character snapshot and a FreePoints count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AddAttrPointResponseDto
{
    public bool Success { get; set; }
    public CharacterDto? Character { get; set; }
    public int FreePoints { get; set; }
    public string? Reason { get; set; }
}
