/*
 * Fusion request: the two pet ids, the chosen skills, and the acting character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetFusionRequestDto
{
    public long MainPetId { get; set; }
    public long SubPetId { get; set; }
    public List<string> ChosenSkills { get; set; } = new();
    public long CharacterId { get; set; }
}
