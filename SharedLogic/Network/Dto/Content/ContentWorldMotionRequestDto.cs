/*
 * Requests a world motion: an Operation string that defaults to empty, optional coordinates,
 * heading, dash and pressed values, and an optional view rectangle, under a RequestId and a
 * ScopeToken.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentWorldMotionRequestDto
{
    public string? RequestId { get; set; }
    public string? ScopeToken { get; set; }
    public string Operation { get; set; } = "";
    public double? X { get; set; }
    public double? Y { get; set; }
    public int? Heading { get; set; }
    public bool? Dash { get; set; }
    public bool? Pressed { get; set; }
    public ContentWorldViewDto? View { get; set; }
}
