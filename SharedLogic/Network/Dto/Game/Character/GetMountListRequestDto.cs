/*
 * Asks for the mount list of one character by id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetMountListRequestDto
{
    public long CharacterId { get; set; }
}
