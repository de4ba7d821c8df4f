/*
 * Feed meter progress: target name, current and target points, a completion flag, and the accepted
 * items.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentFeedMeterDataDto
{
    public string? TargetName { get; set; }
    public int TargetPoints { get; set; }
    public int CurrentPoints { get; set; }
    public bool Completed { get; set; }
    public List<ContentFeedAcceptedItemDto>? AcceptedItems { get; set; }
}
