/*
 * Asks for the Minglei monsters on map MapId to be refreshed.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RefreshMingleiRequestDto
{
    public int MapId { get; set; }
}
