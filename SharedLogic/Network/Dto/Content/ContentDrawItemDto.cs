/*
 * One drawable item entry with a display name and an item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentDrawItemDto
{
    public string Name { get; set; } = "";
    public int ItemId { get; set; }
}
