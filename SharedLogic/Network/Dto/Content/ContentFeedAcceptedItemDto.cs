namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentFeedAcceptedItemDto
{
    public int ItemId { get; set; }
}
