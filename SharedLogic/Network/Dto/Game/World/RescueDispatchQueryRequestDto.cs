/*
 * Opens the rescue and dispatch state on a chosen starting tab.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RescueDispatchQueryRequestDto
{
    public int InitialTab { get; set; }
}
