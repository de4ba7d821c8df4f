/*
 * Reply carrying only a success flag and the optional updated character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class LingShiTraitResponseDto
{
    public bool Success { get; set; }
    public CharacterDto? Character { get; set; }
}
