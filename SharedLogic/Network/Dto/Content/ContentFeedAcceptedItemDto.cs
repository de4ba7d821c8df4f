/*
 * An item a feed meter accepts, with the points each unit is worth.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentFeedAcceptedItemDto
{
    public int ItemId { get; set; }
    public string? Name { get; set; }
    public int PointsPerUnit { get; set; }
}
