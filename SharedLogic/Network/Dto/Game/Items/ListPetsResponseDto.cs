/*
 * Pet list reply; Pets and ModelBindings are separate nullable lists.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ListPetsResponseDto
{
    public bool Success { get; set; }
    public List<PetListItemDto>? Pets { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
