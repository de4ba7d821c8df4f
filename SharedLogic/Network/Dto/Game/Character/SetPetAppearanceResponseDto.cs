/*
 * Appearance outcome: theme and shape ids as plain ints, success, an optional model view and
 * bindings, and a reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetPetAppearanceResponseDto
{
    public int MengyingThemeId { get; set; }
    public int ChildJinyiShapeId { get; set; }
    public bool Success { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public string? Reason { get; set; }
}
