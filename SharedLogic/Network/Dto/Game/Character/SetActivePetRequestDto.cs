/*
 * Makes a character's pet active or inactive, as SetActive says.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetActivePetRequestDto
{
    public long PetId { get; set; }
    public long CharacterId { get; set; }
    public bool SetActive { get; set; }
}
