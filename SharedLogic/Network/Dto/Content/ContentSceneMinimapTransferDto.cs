/*
 * Holds one minimap transfer entry: float X and Y, and a Name that defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSceneMinimapTransferDto
{
    public float X { get; set; }
    public float Y { get; set; }
    public string Name { get; set; } = "";
}
