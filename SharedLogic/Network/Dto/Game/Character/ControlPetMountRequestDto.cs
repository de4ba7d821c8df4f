/*
 * Names a character, a mount and a pet by long ids for a pet-mount control request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ControlPetMountRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public long PetId { get; set; }
}
