/*
 * Names a window to open by its WindowId; see PanelRegistry for the ids.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class OpenPanelDto
{
    public int WindowId { get; set; }
}
