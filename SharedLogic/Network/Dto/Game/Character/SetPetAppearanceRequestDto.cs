/*
 * Sets a pet's MengyingThemeId and ChildJinyiShapeId; both are nullable, so either may be left
 * out.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetPetAppearanceRequestDto
{
    public long PetId { get; set; }
    public int? MengyingThemeId { get; set; }
    public int? ChildJinyiShapeId { get; set; }
}
